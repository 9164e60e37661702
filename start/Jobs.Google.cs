// Google jobs, behind the gate, against the Google stand-in (README: the service and the setting
// ANTLION_GOOGLE_HOST). Google Workbook, Table In and Table Out run their components' workers
// (StartCreate, StartRead, StartWrite) as SolveInstance starts them after the gate, and print what
// the outputs would carry; Google Sign Out is the menu item.
using System.Collections.Specialized;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Antlion.Contract;
using Antlion.Logic;
using Antlion.Shell;
using Grasshopper.Kernel;

internal static partial class Jobs
{
    private const BindingFlags Inside = BindingFlags.Instance | BindingFlags.NonPublic;

    private static object Inner(object c, string field) => c.GetType().GetField(field, Inside).GetValue(c);

    // Starts the worker on a component placed on a document, and waits until it is no longer busy.
    private static T Worker<T>(T c, string start, params object[] args) where T : GH_Component
    {
        new GH_Document().AddObject(c, false);
        typeof(T).GetMethod(start, Inside).Invoke(c, args);
        while ((bool)Inner(c, "_busy")) Thread.Sleep(50);
        foreach (var w in (IEnumerable<Warning>)Inner(c, "_warnings")) Print(w.level + " " + w.code, w.message);
        return c;
    }

    // The client pair the components use (SheetCredentials), and the backend they make from it.
    private static string Cred(string name) => (string)typeof(AntlionComponent).Assembly.GetType("Antlion.Shell.SheetCredentials")
        .GetProperty(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
    private static GoogleSheetsBackend Google() => new GoogleSheetsBackend(Cred("ClientId"), Cred("ClientSecret"));

    // The Book Google Workbook hands on when it connects to the workbook id given (none without Book).
    private static SheetSource GoogleBook(Args a) => !a.Has("Book") ? null
        : (SheetSource)Inner(Worker(new AntlionWorkbookComponent(), "StartCreate", "CONNECT", "", a.Text("Book", ""), null, null, null), "_book");

    private static SheetBook ReadGoogle(SheetSource book) => (SheetBook)Inner(Worker(new AntlionTableInComponent(), "StartRead", book), "_book");

    // Mono's browser launch never starts a browser (SignInAsync's Process.Start fails there), so
    // the consent is given here as a browser would give it: the consent page's code, traded with
    // the PKCE verifier, gives the refresh token the sign-in saves. Then Google Workbook's SIGN_IN.
    [Job("Google Sign In")]
    private static void GoogleSignIn(Args a)
    {
        string host = Environment.GetEnvironmentVariable("ANTLION_GOOGLE_HOST"), verifier = new string('v', 43), redirect = "http://127.0.0.1:9/", challenge;
        using (var sha = SHA256.Create()) challenge = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var consent = (HttpWebRequest)WebRequest.Create($"{host}/o/oauth2/v2/auth?client_id={Cred("ClientId")}&redirect_uri={Uri.EscapeDataString(redirect)}" +
            $"&response_type=code&scope={Uri.EscapeDataString(GoogleAuth.Scope)}&code_challenge={challenge}&code_challenge_method=S256&state=s");
        consent.AllowAutoRedirect = false;
        string code;
        using (var res = consent.GetResponse()) code = Regex.Match(res.Headers["Location"], "code=([^&]+)").Groups[1].Value;
        using var web = new WebClient();
        var json = Encoding.UTF8.GetString(web.UploadValues(host + "/token", new NameValueCollection
        {
            ["code"] = code, ["client_id"] = Cred("ClientId"), ["client_secret"] = Cred("ClientSecret"),
            ["redirect_uri"] = redirect, ["grant_type"] = "authorization_code", ["code_verifier"] = verifier,
        }));
        TokenStore.Save(Regex.Match(json, "\"refresh_token\":\"([^\"]+)\"").Groups[1].Value);
        GoogleWorkbook(new Args(new[] { "Action Mode=SIGN_IN" }));
        Print("token stored", TokenStore.Exists);
    }

    [Job("Google Workbook")]
    private static void GoogleWorkbook(Args a)
    {
        Console.WriteLine("Google Workbook");
        var c = Worker(new AntlionWorkbookComponent(), "StartCreate", a.Text("Action Mode", "CONNECT").Trim().ToUpperInvariant().Replace(' ', '_'),
            a.Text("Workbook Name", "").Trim(), a.Text("Workbook URL", "").Trim(), null, a.Point("Focal Point"), a.Curve("Base Line"));
        var book = (SheetSource)Inner(c, "_book");
        Print("Book", book == null ? "none" : $"{book.backend} {book.id} project {book.project_id} schema {book.schema_version}");
        Print("URL", book?.url ?? "");
        Print("signed in", GoogleAuth.HasStoredToken);
        if (book != null && a.Text("Workbook URL", "").Length == 0)
            foreach (var p in Google().ReadPagesAsync(book, SheetTemplate.Pages, CancellationToken.None).GetAwaiter().GetResult().pages.Values)
                Print("page " + p.name, $"{p.headers.Count(h => h.Length > 0)} headers, {p.rows.Count} rows");
    }

    // Rows=tread,riser,tier;... are typed into 10_INPUT_SECTION (and Tier=... into 12_INPUT_TIER)
    // as a user would in the browser, then Table In reads the input pages.
    [Job("Google Table In")]
    private static void GoogleTableIn(Args a)
    {
        var book = GoogleBook(a);
        if (a.Has("Rows") && book != null) Type(book.id, "10_INPUT_SECTION!A2", a.Text("Rows", ""));
        if (a.Has("Tier") && book != null) Type(book.id, "12_INPUT_TIER!A2", a.Text("Tier", ""));
        Console.WriteLine("Google Table In");
        var read = ReadGoogle(book);
        var warnings = new List<Warning>();
        var inputs = SheetReader.Read(read, warnings);
        Print("Book", read == null ? "none" : $"{read.pages.Count} pages, project {read.project_id}, schema {read.schema_version}");
        Print("Inputs", inputs.summary);
        Print("rows (tread/riser/tier)", inputs.rows.Select(r => $"{r.tread_depth}/{r.riser_height}/{r.tier_label}"));
        Print("tiers", inputs.tiers.Select(t => $"{t.tier_index} {t.tier_label} {t.start_mode}"));
        foreach (var w in warnings) Print(w.level + " " + w.code, w.message);
    }

    // The workbook's inputs read as Table In reads them, through Table Section, Section analysis and
    // C-value Tread (Jobs.Table.cs TableResults), then written by Table Out.
    [Job("Google Table Out")]
    private static void GoogleTableOut(Args a)
    {
        var book = GoogleBook(a);
        var results = TableResults(a, ReadGoogle(book));
        Console.WriteLine("Google Table Out");
        var c = Worker(new AntlionTableOutComponent(), "StartWrite", book, results);
        Print("Written", ((string)Inner(c, "_written")).Split('\n'));
        Print("blocks / rows", $"{Inner(c, "_blocks")} / {Inner(c, "_rows")}");
        if (book != null) PrintResultPages(page => GoogleGrid(book.id, page));
    }

    [Job("Google Sign Out")]
    private static void GoogleSignOut(Args a)
    {
        Console.WriteLine("Google Sign Out");
        Print("token stored before", TokenStore.Exists);
        GoogleAuth.SignOut();
        Print("token stored after", TokenStore.Exists);
    }

    // A page's cells as values.get answers them.
    private static List<List<string>> GoogleGrid(string id, string page)
    {
        using var web = new WebClient();
        web.Headers[HttpRequestHeader.Authorization] = "Bearer " + GoogleAuth.AcquireAsync(Cred("ClientId"), Cred("ClientSecret"), CancellationToken.None).GetAwaiter().GetResult();
        var json = System.Text.Json.JsonDocument.Parse(web.DownloadString($"{Environment.GetEnvironmentVariable("ANTLION_GOOGLE_HOST")}/v4/spreadsheets/{id}/values/{Uri.EscapeDataString(page)}"));
        return json.RootElement.TryGetProperty("values", out var v) ? v.EnumerateArray().Select(r => r.EnumerateArray().Select(x => x.ToString()).ToList()).ToList() : new List<List<string>>();
    }

    // values.update with USER_ENTERED, as the browser sends a user's edit; rows a,b,c;d,e,f.
    private static void Type(string id, string range, string rows)
    {
        using var web = new WebClient();
        web.Headers[HttpRequestHeader.Authorization] = "Bearer " + GoogleAuth.AcquireAsync(Cred("ClientId"), Cred("ClientSecret"), CancellationToken.None).GetAwaiter().GetResult();
        web.Headers[HttpRequestHeader.ContentType] = "application/json";
        var values = "[" + string.Join(",", rows.Split(';').Select(r => "[" + string.Join(",", r.Split(',').Select(v => "\"" + v.Trim() + "\"")) + "]")) + "]";
        web.UploadString($"{Environment.GetEnvironmentVariable("ANTLION_GOOGLE_HOST")}/v4/spreadsheets/{id}/values/{Uri.EscapeDataString(range)}?valueInputOption=USER_ENTERED",
            "PUT", "{\"values\":" + values + "}");
    }
}
