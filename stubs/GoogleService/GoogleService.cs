// Stand-in for Google's OAuth sign-in and the Google Sheets v4 API (not the real services), on
// 127.0.0.1, for the calls GoogleAuth and GoogleSheetsBackend make. Sign-in: the consent page sends
// the browser straight back to the loopback address it was given, with a code, as a user who agrees;
// the token endpoint trades that code (checking the PKCE verifier) or a refresh token it issued for
// an access token. Sheets: spreadsheets live in
// memory; create, get (with its field mask), batchUpdate (pages, locale, frozen rows, protected
// ranges, conditional rules; other formatting is checked for its page and not kept), and values get,
// batchGet, clear, update and batchUpdate answer from what was written, in A1 ranges. Formulas are
// kept as written but read back blank: the stand-in computes none.
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GoogleService;

public static class Program
{
    // GoogleService.exe [port]: serves http://127.0.0.1:port/ (default 8085) until stopped.
    public static void Main(string[] args)
    {
        using var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 8085);
        Console.WriteLine("Google stand-in on " + server.BaseUrl);
        Thread.Sleep(Timeout.Infinite);
    }
}

public sealed class Server : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, (string Client, string Redirect, string Challenge)> _codes = new();
    private readonly Dictionary<string, string> _refresh = new();      // refresh token -> client id
    private readonly Dictionary<string, DateTime> _access = new();     // access token -> expiry
    private readonly Dictionary<string, Book> _books = new();

    public string BaseUrl { get; }

    public Server(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        Task.Run(Loop);
    }

    public void Dispose() { try { _listener.Close(); } catch (ObjectDisposedException) { } }

    private async Task Loop()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private sealed class Reply : Exception
    {
        public readonly int Status; public readonly string Kind;
        public Reply(int status, string message, string kind = "INVALID_ARGUMENT") : base(message) { Status = status; Kind = kind; }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        int status = 200;
        string body, location = null;
        try
        {
            string path = req.RawUrl.Split('?')[0], text;
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
            lock (_gate)
            {
                if (path == "/o/oauth2/v2/auth") { location = Consent(req.QueryString); status = 302; body = ""; }
                else if (path == "/token" && req.HttpMethod == "POST") (status, body) = Token(Form(text));
                else if (!path.StartsWith("/v4/spreadsheets")) throw new Reply(404, "Not found: " + path, "NOT_FOUND");
                else if (!Authorised(req.Headers["Authorization"])) throw new Reply(401, "Request had invalid authentication credentials.", "UNAUTHENTICATED");
                else body = Sheets(req.HttpMethod, path.Substring("/v4/spreadsheets".Length), req.QueryString, text).ToJsonString();
            }
        }
        catch (Exception e)
        {
            var reply = e as Reply ?? new Reply(400, "Invalid request: " + e.Message);
            status = reply.Status;
            body = new JsonObject { ["error"] = new JsonObject { ["code"] = status, ["message"] = reply.Message, ["status"] = reply.Kind } }.ToJsonString();
        }
        var res = ctx.Response;
        res.StatusCode = status;
        if (location != null) res.AddHeader("Location", location);
        res.ContentType = "application/json; charset=UTF-8";
        var bytes = Encoding.UTF8.GetBytes(body);
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes, 0, bytes.Length);
        res.Close();
    }

    // ---- sign-in ----

    // The consent page: the user is taken to agree at once.
    private string Consent(NameValueCollection q)
    {
        string redirect = q["redirect_uri"] ?? "", client = q["client_id"] ?? "";
        if (!Regex.IsMatch(redirect, @"^http://127\.0\.0\.1:\d+/$") || client.Length == 0 ||
            q["response_type"] != "code" || q["code_challenge_method"] != "S256")
            throw new Reply(400, "invalid_request: redirect_uri, client_id, response_type or code_challenge_method");
        var code = NewId();
        _codes[code] = (client, redirect, q["code_challenge"] ?? "");
        return redirect + "?state=" + Uri.EscapeDataString(q["state"] ?? "") + "&code=" + code + "&scope=" + Uri.EscapeDataString(q["scope"] ?? "");
    }

    private (int, string) Token(Dictionary<string, string> f)
    {
        string Get(string k) => f.TryGetValue(k, out var v) ? v : "";
        string client = Get("client_id");
        switch (Get("grant_type"))
        {
            case "authorization_code":
                if (!_codes.TryGetValue(Get("code"), out var c) || c.Client != client ||
                    c.Redirect != Get("redirect_uri") || c.Challenge != S256(Get("code_verifier")))
                    return Refuse("invalid_grant", "Malformed auth code.");
                _codes.Remove(Get("code"));         // a code is good for one exchange
                var refresh = NewId();
                _refresh[refresh] = client;
                return (200, Issue(refresh));
            case "refresh_token":
                return _refresh.TryGetValue(Get("refresh_token"), out var owner) && owner == client
                    ? (200, Issue(null)) : Refuse("invalid_grant", "Token has been expired or revoked.");
            default:
                return Refuse("unsupported_grant_type", "Invalid grant_type: " + Get("grant_type"));
        }
    }

    private static (int, string) Refuse(string error, string text) =>
        (400, new JsonObject { ["error"] = error, ["error_description"] = text }.ToJsonString());

    private string Issue(string refresh)
    {
        var access = NewId();
        _access[access] = DateTime.UtcNow.AddHours(1);
        var o = new JsonObject { ["access_token"] = access, ["expires_in"] = 3599, ["token_type"] = "Bearer" };
        if (refresh != null) o["refresh_token"] = refresh;
        return o.ToJsonString();
    }

    private bool Authorised(string header) =>
        header != null && header.StartsWith("Bearer ") &&
        _access.TryGetValue(header.Substring(7), out var until) && DateTime.UtcNow < until;

    // ---- Sheets ----

    private sealed class Book
    {
        public JsonObject Meta;              // the spreadsheet as spreadsheets.get returns it, without values
        public readonly Dictionary<int, List<List<Cell>>> Grids = new();
        public int NextSheet, NextRule;
    }

    // A stored cell: its text and kind, s(tring), n(umber), b(oolean) or f(ormula).
    private sealed class Cell { public string Text = ""; public char Kind = 's'; }

    private JsonNode Sheets(string method, string path, NameValueCollection q, string text)
    {
        if (path == "" && method == "POST") return Create(JsonNode.Parse(text));
        var m = Regex.Match(path, @"^/([A-Za-z0-9_-]+)(?::(batchUpdate)|/values(?::(batchGet|batchUpdate)|/([^/:]+)(:clear)?))?$");
        if (!m.Success) throw new Reply(404, "Not found: " + path, "NOT_FOUND");
        if (!_books.TryGetValue(m.Groups[1].Value, out var book)) throw new Reply(404, "Requested entity was not found.", "NOT_FOUND");
        string op = m.Groups[2].Success ? "batchUpdate" : m.Groups[3].Success ? "values:" + m.Groups[3].Value
            : m.Groups[4].Success ? (m.Groups[5].Success ? "clear" : "values") : "get";
        string range = m.Groups[4].Success ? Uri.UnescapeDataString(m.Groups[4].Value) : "";
        var reply = new JsonObject { ["spreadsheetId"] = m.Groups[1].Value };
        switch (method + " " + op)
        {
            case "GET get":
                return Filter(book.Meta, Mask.Parse(q["fields"] ?? ""));
            case "POST batchUpdate":
                reply["replies"] = BatchUpdate(book, JsonNode.Parse(text)["requests"].AsArray());
                return reply;
            case "GET values":
                return Read(book, range, q["valueRenderOption"] == "UNFORMATTED_VALUE");
            case "GET values:batchGet":
            {
                bool raw = q["valueRenderOption"] == "UNFORMATTED_VALUE";
                var ranges = q.GetValues("ranges") ?? new string[0];
                foreach (var r in ranges) Bounds(book, r);      // one unknown range fails the whole read
                reply["valueRanges"] = new JsonArray(ranges.Select(r => (JsonNode)Read(book, r, raw)).ToArray());
                return reply;
            }
            case "POST clear":
            {
                var b = Bounds(book, range);
                var grid = book.Grids[b.Id];
                for (int r = b.R0; r < Math.Min(b.R1, grid.Count); r++)
                    for (int c = b.C0; c < Math.Min(b.C1, grid[r].Count); c++) grid[r][c] = null;
                reply["clearedRange"] = range;
                return reply;
            }
            case "PUT values":
                reply["updatedCells"] = Write(book, range, JsonNode.Parse(text)["values"], UserEntered(q["valueInputOption"]));
                return reply;
            case "POST values:batchUpdate":
            {
                var body = JsonNode.Parse(text);
                bool entered = UserEntered((string)body["valueInputOption"]);
                var data = body["data"].AsArray();
                foreach (var d in data) Bounds(book, (string)d["range"]);
                reply["totalUpdatedCells"] = data.Sum(d => Write(book, (string)d["range"], d["values"], entered));
                return reply;
            }
        }
        throw new Reply(404, "Not found: " + method + " " + path, "NOT_FOUND");
    }

    private static bool UserEntered(string option) => option switch
    {
        "RAW" => false,
        "USER_ENTERED" => true,
        _ => throw new Reply(400, "'valueInputOption' is required but not specified"),
    };

    private JsonNode Create(JsonNode body)
    {
        var id = NewId();
        var book = new Book();
        book.Meta = new JsonObject
        {
            ["spreadsheetId"] = id,
            ["properties"] = new JsonObject { ["title"] = (string)body["properties"]?["title"] ?? "Untitled spreadsheet", ["locale"] = "en_US" },
            ["sheets"] = new JsonArray(),
            ["spreadsheetUrl"] = BaseUrl + "/spreadsheets/d/" + id + "/edit",
        };
        var pages = body["sheets"]?.AsArray().Select(s => s["properties"].AsObject()).ToList() ?? new List<JsonObject>();
        if (pages.Count == 0) pages.Add(new JsonObject { ["title"] = "Sheet1" });
        foreach (var p in pages) AddSheet(book, book.Meta["sheets"].AsArray(), p);
        _books[id] = book;
        return book.Meta.DeepClone();
    }

    // addSheet: a title not yet taken, at the index asked for (default last); ids count up from 0.
    private static JsonObject AddSheet(Book book, JsonArray sheets, JsonObject p)
    {
        string title = (string)p["title"] ?? "Sheet" + (sheets.Count + 1);
        if (IndexOf(sheets, title) >= 0) throw new Reply(400, $"A sheet with the name \"{title}\" already exists. Please enter another name.");
        int index = Math.Min((int?)p["index"] ?? sheets.Count, sheets.Count), id = book.NextSheet++;
        var props = new JsonObject
        {
            ["sheetId"] = id, ["title"] = title, ["index"] = index, ["sheetType"] = "GRID",
            ["gridProperties"] = new JsonObject { ["rowCount"] = 1000, ["columnCount"] = 26 },
        };
        if ((bool?)p["hidden"] == true) props["hidden"] = true;
        sheets.Insert(index, new JsonObject { ["properties"] = props });
        for (int i = 0; i < sheets.Count; i++) sheets[i]["properties"]["index"] = i;
        book.Grids[id] = new List<List<Cell>>();
        return props;
    }

    // A batch applies whole or not at all: it works on a copy that replaces the book's at the end.
    private static JsonArray BatchUpdate(Book book, JsonArray requests)
    {
        var meta = book.Meta.DeepClone().AsObject();
        var sheets = meta["sheets"].AsArray();
        var replies = new JsonArray();
        foreach (var request in requests)
        {
            var only = request.AsObject().Single();
            string kind = only.Key;
            var r = only.Value;
            JsonObject Page() => SheetOf(sheets, SheetIdIn(r));
            JsonNode reply = null;
            switch (kind)
            {
                case "addSheet":
                    reply = new JsonObject { ["addSheet"] = new JsonObject { ["properties"] = AddSheet(book, sheets, r["properties"].AsObject()).DeepClone() } };
                    break;
                case "updateSpreadsheetProperties":
                    SetFields(meta["properties"].AsObject(), r["properties"].AsObject(), (string)r["fields"]);
                    break;
                case "updateSheetProperties":
                    SetFields(Page()["properties"].AsObject(), r["properties"].AsObject(), (string)r["fields"]);
                    break;
                case "addProtectedRange":
                {
                    var range = r["protectedRange"].DeepClone().AsObject();
                    range["protectedRangeId"] = book.NextRule++;
                    List(Page(), "protectedRanges").Add(range);
                    break;
                }
                case "addConditionalFormatRule":
                {
                    var rules = List(Page(), "conditionalFormats");
                    rules.Insert(Math.Min((int?)r["index"] ?? 0, rules.Count), r["rule"].DeepClone());
                    break;
                }
                case "updateConditionalFormatRule":
                {
                    var rules = List(Page(), "conditionalFormats");
                    int at = (int)r["index"];
                    if (at < 0 || at >= rules.Count) throw new Reply(400, $"No conditional format on sheet {SheetIdIn(r)} at index {at}.");
                    rules[at] = r["rule"].DeepClone();
                    break;
                }
                case "repeatCell": case "mergeCells": case "unmergeCells": case "autoResizeDimensions":
                case "updateDimensionProperties": case "setDataValidation":
                    Page();                          // formatting is not kept; its page must exist
                    break;
                default:
                    throw new Reply(400, $"Invalid JSON payload received. Unknown name \"{kind}\".");
            }
            replies.Add(reply ?? new JsonObject());
        }
        book.Meta = meta;
        return replies;
    }

    // Copies the comma-separated dotted field paths from source to target; a path the source lacks is removed.
    private static void SetFields(JsonObject target, JsonObject source, string fields)
    {
        foreach (var path in (fields ?? "").Split(',').Select(f => f.Trim().Split('.')))
        {
            JsonObject t = target, s = source;
            for (int i = 0; i < path.Length - 1; i++)
            {
                if (t[path[i]] is not JsonObject next) t[path[i]] = next = new JsonObject();
                t = next;
                s = s?[path[i]] as JsonObject;
            }
            var value = s?[path[^1]];
            if (value is null) t.Remove(path[^1]); else t[path[^1]] = value.DeepClone();
        }
    }

    private static JsonArray List(JsonObject sheet, string name)
    {
        if (sheet[name] is not JsonArray list) sheet[name] = list = new JsonArray();
        return list;
    }

    private static int SheetIdIn(JsonNode n) => n switch
    {
        JsonObject o => o.TryGetPropertyValue("sheetId", out var id) ? (int)id
            : o.Select(kv => kv.Value).Where(v => v is JsonObject || v is JsonArray).Select(SheetIdIn).Where(i => i >= 0).DefaultIfEmpty(-1).First(),
        JsonArray a => a.Select(SheetIdIn).Where(i => i >= 0).DefaultIfEmpty(-1).First(),
        _ => -1,
    };

    private static JsonObject SheetOf(JsonArray sheets, int id) =>
        sheets.Select(s => s.AsObject()).FirstOrDefault(s => (int)s["properties"]["sheetId"] == id)
        ?? throw new Reply(400, "No grid with id: " + id);

    private static int IndexOf(JsonArray sheets, string title)
    {
        for (int i = 0; i < sheets.Count; i++) if ((string)sheets[i]["properties"]["title"] == title) return i;
        return -1;
    }

    // "Page", "Page!B7", "'It''s'!A1:C9": the page's sheet id and the cell bounds, 0-based with
    // the end excluded; a range with no cells is the whole page.
    private static (int Id, string Title, int R0, int C0, int R1, int C1) Bounds(Book book, string a1)
    {
        int bang = a1.LastIndexOf('!');
        string title = bang < 0 ? a1 : a1.Substring(0, bang), cells = bang < 0 ? "" : a1.Substring(bang + 1);
        if (title.Length > 1 && title[0] == '\'' && title[^1] == '\'') title = title.Substring(1, title.Length - 2).Replace("''", "'");
        var sheets = book.Meta["sheets"].AsArray();
        int at = IndexOf(sheets, title);
        var m = Regex.Match(cells, @"^(?:([A-Z]*)(\d*)(?:(:)([A-Z]*)(\d*))?)$");
        if (at < 0 || !m.Success) throw new Reply(400, "Unable to parse range: " + a1);
        int Col(Group g, int open) => g.Value.Length == 0 ? open : g.Value.Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1) - 1;
        int Row(Group g, int open) => g.Value.Length == 0 ? open : int.Parse(g.Value) - 1;
        int r0 = Row(m.Groups[2], 0), c0 = Col(m.Groups[1], 0);
        bool single = cells.Length > 0 && !m.Groups[3].Success;
        return ((int)sheets[at]["properties"]["sheetId"], title, r0, c0,
            single ? r0 + 1 : Row(m.Groups[5], int.MaxValue - 1) + 1, single ? c0 + 1 : Col(m.Groups[4], int.MaxValue - 1) + 1);
    }

    private static int Write(Book book, string range, JsonNode values, bool userEntered)
    {
        var b = Bounds(book, range);
        var grid = book.Grids[b.Id];
        int n = 0;
        var rows = values?.AsArray() ?? new JsonArray();
        for (int r = 0; r < rows.Count; r++)
        {
            var cells = rows[r].AsArray();
            for (int c = 0; c < cells.Count; c++)
            {
                if (cells[c] is null) continue;       // a null leaves the cell as it is
                while (grid.Count <= b.R0 + r) grid.Add(new List<Cell>());
                var row = grid[b.R0 + r];
                while (row.Count <= b.C0 + c) row.Add(null);
                row[b.C0 + c] = ToCell(cells[c], userEntered);
                n++;
            }
        }
        return n;
    }

    // RAW keeps text as text; USER_ENTERED reads "=..." as a formula and numbers and booleans as such.
    private static Cell ToCell(JsonNode v, bool userEntered)
    {
        switch (v.GetValueKind())
        {
            case JsonValueKind.Number: return new Cell { Text = v.ToJsonString(), Kind = 'n' };
            case JsonValueKind.True: case JsonValueKind.False: return new Cell { Text = (bool)v ? "TRUE" : "FALSE", Kind = 'b' };
        }
        string s = (string)v;
        if (!userEntered) return new Cell { Text = s };
        if (s.StartsWith("=")) return new Cell { Text = s, Kind = 'f' };
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return new Cell { Text = s, Kind = 'n' };
        return bool.TryParse(s, out var flag) ? new Cell { Text = flag ? "TRUE" : "FALSE", Kind = 'b' } : new Cell { Text = s };
    }

    // A value range as Google answers it: rows and cells past the last value left out, an empty
    // range without "values"; UNFORMATTED_VALUE gives numbers and booleans as JSON ones.
    private static JsonObject Read(Book book, string range, bool unformatted)
    {
        var b = Bounds(book, range);
        var grid = book.Grids[b.Id];
        var rows = new List<JsonArray>();
        for (int r = b.R0; r < Math.Min(b.R1, grid.Count); r++)
        {
            var cells = new List<JsonNode>();
            for (int c = b.C0; c < Math.Min(b.C1, grid[r].Count); c++)
            {
                var cell = grid[r][c];
                cells.Add(cell == null || cell.Kind == 'f' ? "" : !unformatted || cell.Kind == 's' ? cell.Text
                    : cell.Kind == 'b' ? cell.Text == "TRUE" : JsonNode.Parse(cell.Text));
            }
            while (cells.Count > 0 && cells[^1].GetValueKind() == JsonValueKind.String && (string)cells[^1] == "") cells.RemoveAt(cells.Count - 1);
            rows.Add(new JsonArray(cells.ToArray()));
        }
        while (rows.Count > 0 && rows[^1].Count == 0) rows.RemoveAt(rows.Count - 1);
        int width = rows.Count == 0 ? 1 : rows.Max(r => r.Count);
        string title = Regex.IsMatch(b.Title, "^[A-Za-z_][A-Za-z0-9_]*$") ? b.Title : "'" + b.Title.Replace("'", "''") + "'";
        var o = new JsonObject
        {
            ["range"] = $"{title}!{Ref(b.R0, b.C0)}:{Ref(b.R0 + Math.Max(rows.Count, 1) - 1, b.C0 + Math.Max(width, 1) - 1)}",
            ["majorDimension"] = "ROWS",
        };
        if (rows.Count > 0) o["values"] = new JsonArray(rows.ToArray());
        return o;
    }

    private static string Ref(int row, int col)
    {
        var letters = "";
        for (int c = col + 1; c > 0; c = (c - 1) / 26) letters = (char)('A' + (c - 1) % 26) + letters;
        return letters + (row + 1);
    }

    // A field mask such as "sheets(properties(title,sheetId),protectedRanges)" as a tree; an
    // empty node keeps the whole value.
    private sealed class Mask : Dictionary<string, Mask>
    {
        public static Mask Parse(string s) { int i = 0; return Parse(s, ref i); }

        private static Mask Parse(string s, ref int i)
        {
            var node = new Mask();
            while (i < s.Length && s[i] != ')')
            {
                var at = node;
                while (true)
                {
                    int start = i;
                    while (i < s.Length && ",.()".IndexOf(s[i]) < 0) i++;
                    var name = s.Substring(start, i - start).Trim();
                    if (!at.TryGetValue(name, out var child)) at[name] = child = new Mask();
                    at = child;
                    if (i < s.Length && s[i] == '.') { i++; continue; }
                    break;
                }
                if (i < s.Length && s[i] == '(') { i++; foreach (var kv in Parse(s, ref i)) at[kv.Key] = kv.Value; i++; }
                if (i < s.Length && s[i] == ',') i++;
            }
            return node;
        }
    }

    private static JsonNode Filter(JsonNode n, Mask m) => n switch
    {
        _ when m.Count == 0 => n?.DeepClone(),
        JsonArray a => new JsonArray(a.Select(x => Filter(x, m)).ToArray()),
        JsonObject o => new JsonObject(m.Where(kv => o.ContainsKey(kv.Key))
            .Select(kv => new KeyValuePair<string, JsonNode>(kv.Key, Filter(o[kv.Key], kv.Value)))),
        _ => n?.DeepClone(),
    };

    // ---- helpers ----

    private static Dictionary<string, string> Form(string body)
    {
        var form = new Dictionary<string, string>();
        foreach (var pair in body.Split('&').Where(p => p.Length > 0).Select(p => p.Split(new[] { '=' }, 2)))
            form[Uri.UnescapeDataString(pair[0].Replace('+', ' '))] = pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "";
        return form;
    }

    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string S256(string verifier)
    {
        using var sha = SHA256.Create();
        return B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
    }

    private static string NewId()
    {
        var b = new byte[24];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return B64Url(b);
    }
}
