/*
 * Runs sign-in and the three spreadsheet operations against a local Server. Each test points
 * ANTLION_GOOGLE_HOST at the server and XDG_CONFIG_HOME at a new temp folder, then undoes both in
 * Dispose. SignIn drives the consent and code exchange by hand and stores the refresh token that
 * GoogleAuth trades for access tokens. NewBook, Edit and Read wrap GoogleSheetsBackend calls and
 * raw values requests. State lives in process-wide environment variables, the static GoogleAuth
 * cache and the token file. That is why the constructor and Dispose both sign out and Dispose
 * checks that no token is left.
 */
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Antlion.Contract;
using Antlion.Logic;
using Antlion.Shell;
using GoogleService;
using Xunit;

namespace Antlion.Tests
{
    // Google Workbook, Table In and Table Out through GoogleSheetsBackend and GoogleAuth, against
    // the Google stand-in on a free 127.0.0.1 port. The token store writes under a fresh application
    // data folder (XDG_CONFIG_HOME) that each test removes, leaving no token behind.
    public sealed class GoogleTests : IDisposable
    {
        /// <summary>
        /// Original values, restored in Dispose.
        /// </summary>
        private readonly string _host = Environment.GetEnvironmentVariable("ANTLION_GOOGLE_HOST");
        private readonly string _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        /// <summary>
        /// A new GUID per test instance, so each test's token store starts empty.
        /// </summary>
        private readonly string _appData = Path.Combine(Path.GetTempPath(), "antlion-google-" + Guid.NewGuid().ToString("N"));
        private readonly Server _google = new Server();
        private readonly GoogleSheetsBackend _backend = new GoogleSheetsBackend(SheetCredentials.ClientId, SheetCredentials.ClientSecret);

        public GoogleTests()
        {
            // The auth and sheet calls follow this variable. The last test repoints it mid-test to
            // reach a second server.
            Environment.SetEnvironmentVariable("ANTLION_GOOGLE_HOST", _google.BaseUrl);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);
            // Drops any cached access or stored token before the test starts.
            GoogleAuth.SignOut();
        }

        public void Dispose()
        {
            GoogleAuth.SignOut();
            _google.Dispose();
            Environment.SetEnvironmentVariable("ANTLION_GOOGLE_HOST", _host);
            // Checked before the folder is deleted and before XDG_CONFIG_HOME is restored, while
            // the token store still looks under this test's folder.
            Assert.False(TokenStore.Exists);
            if (Directory.Exists(_appData)) Directory.Delete(_appData, true);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        }

        /// <summary>
        /// GetAwaiter().GetResult() blocks and rethrows the task's own exception rather than an
        /// AggregateException. That lets Fails catch SheetsException directly.
        /// </summary>
        private static T Wait<T>(Task<T> t) => t.GetAwaiter().GetResult();
        // Mono's browser launch never starts xdg-open (SignInAsync's Process.Start fails there), so
        // the consent is given here as the browser would: the consent page's code, traded with the
        // PKCE verifier, gives the refresh token the sign-in saves.
        private void SignIn()
        {
            // PKCE verifier of at least 43 characters. The redirect is never called, because
            // redirects are not followed, but the token exchange must repeat it.
            const string verifier = "a-verifier-of-forty-three-characters-or-more", redirect = "http://127.0.0.1:9/";
            string challenge;
            // S256 challenge: base64url of the SHA-256 of the verifier.
            using (var sha = SHA256.Create()) challenge = GoogleAuth.B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            var consent = (HttpWebRequest)WebRequest.Create($"{_google.BaseUrl}/o/oauth2/v2/auth?client_id={SheetCredentials.ClientId}" +
                $"&redirect_uri={Uri.EscapeDataString(redirect)}&response_type=code&code_challenge={challenge}&code_challenge_method=S256&state=s");
            // Keeps the redirect response so the code can be read from its Location header.
            consent.AllowAutoRedirect = false;
            string code;
            using (var res = consent.GetResponse()) code = Regex.Match(res.Headers["Location"], "code=([^&]+)").Groups[1].Value;
            using var web = new WebClient();
            // Exchanges the code together with the same verifier and redirect for tokens.
            var json = Encoding.UTF8.GetString(web.UploadValues(_google.BaseUrl + "/token", new NameValueCollection
            {
                ["code"] = code, ["client_id"] = SheetCredentials.ClientId, ["client_secret"] = SheetCredentials.ClientSecret,
                ["redirect_uri"] = redirect, ["grant_type"] = "authorization_code", ["code_verifier"] = verifier,
            }));
            // Stores only the refresh token; Access trades it for an access token on demand.
            TokenStore.Save(Regex.Match(json, "\"refresh_token\":\"([^\"]+)\"").Groups[1].Value);
        }

        /// <summary>
        /// Uses the stored refresh token; the first test shows the result is cached between calls.
        /// </summary>
        private static string Access() => Wait(GoogleAuth.AcquireAsync(SheetCredentials.ClientId, SheetCredentials.ClientSecret, CancellationToken.None));

        // NEW_WORKBOOK as the component runs it: create with the template pages, seed, format.
        private SheetSource NewBook(string projectId = "0123456789ab")
        {
            SignIn();
            // Creates the workbook with the template pages and project id. It is then seeded with
            // version "1.0.0" and formatted, in that order.
            var book = Wait(_backend.CreateWorkbookAsync("Stadium", SheetTemplate.Pages, projectId, CancellationToken.None));
            Wait(_backend.SeedInputPagesAsync(book, SheetTemplate.Seed(projectId, "1.0.0"), CancellationToken.None));
            _backend.ApplyFormatAsync(book, CancellationToken.None).GetAwaiter().GetResult();
            return book;
        }

        // What a user does in the browser: type values into a page (or clear it, with no values).
        private void Edit(string id, string range, string values)
        {
            using var web = new WebClient();
            // Authorised with the same cached access token the backend uses.
            web.Headers[HttpRequestHeader.Authorization] = "Bearer " + Access();
            web.Headers[HttpRequestHeader.ContentType] = "application/json";
            // The range is escaped because it may hold a page name with a cell reference, such as
            // "11_INPUT_SETTINGS!B2".
            var url = $"{_google.BaseUrl}/v4/spreadsheets/{id}/values/{Uri.EscapeDataString(range)}";
            // A null value list clears the range. Otherwise the values are PUT as USER_ENTERED, so
            // they are parsed as if typed.
            if (values == null) web.UploadString(url + ":clear", "POST", "{}");
            else web.UploadString(url + "?valueInputOption=USER_ENTERED", "PUT", "{\"values\":" + values + "}");
        }

        private SheetBook Read(SheetSource book, params string[] pages) => Wait(_backend.ReadPagesAsync(book, pages, CancellationToken.None));

        /// <summary>
        /// Returns the exception so tests can check its Kind, Message or Hint.
        /// </summary>
        private static SheetsException Fails(Action act) => Assert.Throws<SheetsException>(act);

        [Fact]
        public void ASavedSignInIsTradedForAccessThatIsCachedUntilDropped()
        {
            SignIn();
            Assert.True(GoogleAuth.HasStoredToken);
            var first = Access();
            // The second call returns the cached token unchanged.
            Assert.Equal(first, Access());
            GoogleAuth.InvalidateAccess();
            Assert.NotEqual(first, Access());             // a new one from the stored refresh token
        }

        [Fact]
        public void NewWorkbookHasTheTemplatePagesSeededAndFormatted()
        {
            var book = NewBook();
            Assert.Equal(("GSHEET", "1.5", "0123456789ab"), (book.backend, book.schema_version, book.project_id));
            // The URL is built on the server's base address and the workbook id.
            Assert.StartsWith(_google.BaseUrl + "/spreadsheets/d/" + book.id, book.url);
            var pages = Read(book, SheetTemplate.Pages.ToArray()).pages;
            // Compared as ordinally sorted sets, so page order is not tested.
            Assert.Equal(SheetTemplate.Pages.OrderBy(p => p, StringComparer.Ordinal), pages.Keys.OrderBy(p => p, StringComparer.Ordinal));
            // Empty header cells are skipped on both sides.
            Assert.Equal(SheetTemplate.SectionHeaders.Where(h => h.Length > 0), pages["10_INPUT_SECTION"].headers.Where(h => h.Length > 0));
            Assert.Empty(pages["10_INPUT_SECTION"].rows);                     // preview formulas only
            Assert.Equal(SheetTemplate.Settings.Length, pages["11_INPUT_SETTINGS"].rows.Count);
            Assert.Equal("0123456789ab", SheetReader.Lookup(pages["_SCHEMA"], "project_id"));
            Assert.Empty(pages["80_RESULT_ROWS"].rows);
            // The format the stand-in keeps: frozen header rows, protected pages, the OK/POOR rules.
            using var web = new WebClient();
            web.Headers[HttpRequestHeader.Authorization] = "Bearer " + Access();
            // Fetches the raw spreadsheet and indexes its sheets by title to check the formatting.
            var sheets = System.Text.Json.JsonDocument.Parse(web.DownloadString($"{_google.BaseUrl}/v4/spreadsheets/{book.id}")).RootElement
                .GetProperty("sheets").EnumerateArray().ToDictionary(p => p.GetProperty("properties").GetProperty("title").GetString());
            Assert.Equal(3, sheets["86_RESULT_SECTION_CALC"].GetProperty("properties").GetProperty("gridProperties").GetProperty("frozenRowCount").GetInt32());
            Assert.Equal(1, sheets["00_README"].GetProperty("protectedRanges").GetArrayLength());
            Assert.Equal(2, sheets["80_RESULT_ROWS"].GetProperty("conditionalFormats").GetArrayLength());
        }

        [Fact]
        public void ConnectingReadsTheSchemaAndFillsOnlyPagesLeftEmpty()
        {
            // A distinct project id, so reading it back proves the schema page was written.
            var made = NewBook("feedfacecafe");
            // A handle carrying only backend, id and url still reads the schema.
            var handle = new SheetSource { backend = "GSHEET", id = made.id, url = made.url };
            Assert.Equal("feedfacecafe", SheetReader.Lookup(Read(handle, "_SCHEMA").pages["_SCHEMA"], "project_id"));
            // Empties the tier page entirely, while the settings page gets one typed value.
            Edit(made.id, "12_INPUT_TIER", null);
            Edit(made.id, "11_INPUT_SETTINGS!B2", "[[\"777\"]]");
            var filled = Wait(_backend.FillEmptySeedPagesAsync(made, SheetTemplate.Seed("feedfacecafe", "1.0.0"), CancellationToken.None));
            // Only the emptied page is refilled; the settings page, which now holds the user's
            // value, is left alone.
            Assert.Equal(new[] { "12_INPUT_TIER" }, filled);
            var pages = Read(made, "11_INPUT_SETTINGS", "12_INPUT_TIER").pages;
            Assert.Equal(SheetTemplate.TierColumns, pages["12_INPUT_TIER"].headers);
            Assert.Equal("777", pages["11_INPUT_SETTINGS"].rows[0]["value"]);   // the user's value stays
        }

        [Fact]
        public void TableInReadsTheRowsTypedIntoTheInputPages()
        {
            var book = NewBook();
            // Three data rows under the header; the third has an empty riser cell.
            Edit(book.id, "10_INPUT_SECTION!A2", "[[\"800\",\"400\",\"T1\"],[\"800\",\"420\",\"T1\"],[\"850\",\"\",\"T2\"]]");
            var read = Read(book, SheetReader.InputPages.ToArray());
            var warnings = new List<Warning>();
            var inputs = SheetReader.Read(read, warnings);
            Assert.True(inputs.ok);
            Assert.Equal(new[] { 800.0, 800, 850 }, inputs.rows.Select(r => r.tread_depth));
            // An empty riser cell reads as null, not zero.
            Assert.Equal(new double?[] { 400, 420, null }, inputs.rows.Select(r => r.riser_height));
            Assert.Equal(new[] { "T1", "T1", "T2" }, inputs.rows.Select(r => r.tier_label));
            Assert.Equal("0123456789ab", read.project_id);
            Assert.DoesNotContain(warnings, w => w.level == "ERROR");
        }

        [Fact]
        public void TableOutWritesResultBlocksClearingOldRowsAndKeepsTheRunLedger()
        {
            var book = NewBook();
            // Builds one result block whose rows are numbered from 1, each pairing its number with
            // a value.
            ResultBlock Block(params string[] cs) => new ResultBlock
            {
                page = "80_RESULT_ROWS", anchor = "rows", producer = "STD-AN-001",
                headers = new List<string> { "row", "c_value" },
                rows = cs.Select((c, i) => new List<string> { (i + 1).ToString(), c }).ToList(),
            };
            var report = Wait(_backend.WriteBlocksAsync(book, new[] { Block("92.5", "88", "101") }, CancellationToken.None));
            // A null Note is counted as empty.
            Assert.Equal((1, 3, 0, ""), (report.BlocksWritten, report.RowsWritten, report.PagesAdded, report.Note ?? ""));
            // The hash matches a freshly built, equal block, so it depends on the content.
            Assert.Equal(ResultBlockHash.Of(new[] { Block("92.5", "88", "101") }), report.Hash);
            // A second, shorter write of one row.
            Wait(_backend.WriteBlocksAsync(book, new[] { Block("90") }, CancellationToken.None));
            var grid = Read(book, "80_RESULT_ROWS", "_RUN").pages;
            var cells = grid["80_RESULT_ROWS"].rows.SelectMany(r => r.Values).Where(v => v.Length > 0).ToList();
            Assert.Contains("90", cells);
            // The earlier rows are cleared, not just overwritten where they overlap.
            Assert.DoesNotContain("101", cells);
            Assert.NotEmpty(grid["_RUN"].rows);
            // Writing a result block onto an input page throws SheetsException.
            Fails(() => Wait(_backend.WriteBlocksAsync(book, new[] { new ResultBlock { page = "10_INPUT_SECTION", headers = new List<string>() } }, CancellationToken.None)));
        }

        [Fact]
        public void SignOutForgetsTheTokenSoTheNextRunNeedsASignIn()
        {
            SignIn();
            GoogleAuth.SignOut();
            // Signing out deletes the stored token, so Access then asks for sign-in.
            Assert.False(TokenStore.Exists);
            Assert.Equal(SheetsFailure.NeedsSignIn, Fails(() => Access()).Kind);
        }

        [Fact]
        public void AnUnknownSpreadsheetIdFailsTheConnectAsAnHttpError()
        {
            SignIn();
            // No such id exists on the server.
            var e = Fails(() => Read(new SheetSource { backend = "GSHEET", id = "NoSuchSpreadsheetId0123" }, "_SCHEMA"));
            Assert.Equal(SheetsFailure.Http, e.Kind);
            Assert.Contains("404", e.Message);
        }

        [Fact]
        public void ARevokedRefreshTokenIsDroppedSoTheNextRunSignsIn()
        {
            // A refresh token the server never issued.
            TokenStore.Save("revoked-elsewhere");
            Assert.Equal("revoked-elsewhere", TokenStore.TryLoad());
            var e = Fails(() => Access());
            Assert.Equal(SheetsFailure.NeedsSignIn, e.Kind);
            Assert.Contains("invalid_grant", e.Message);
            // The failed refresh also deletes the stored token.
            Assert.False(TokenStore.Exists);
        }

        [Fact]
        public void SeedingRefusesResultPagesAndPagesThatHoldContent()
        {
            var book = NewBook();
            var result = new ResultBlock { page = "81_RESULT_SUMMARY", headers = new List<string> { "a" } };
            // Seeding is refused for a result page.
            Assert.Equal(SheetsFailure.Local, Fails(() => Wait(_backend.SeedInputPagesAsync(book, new[] { result }, CancellationToken.None))).Kind);
            // Seeding again into an already seeded book is refused, with a hint about existing
            // content.
            var again = Fails(() => Wait(_backend.SeedInputPagesAsync(book, SheetTemplate.Seed("0123456789ab", "1.0.0"), CancellationToken.None)));
            Assert.Equal(SheetsFailure.Local, again.Kind);
            Assert.Contains("already has content", again.Hint);
        }

        [Fact]
        public void StatusesMapToFailureClassesAndA401DropsTheCachedAccess()
        {
            // 403 and 429 both map to Forbidden, and any other unlisted status such as 500 maps to
            // Http.
            Assert.Equal(new[] { SheetsFailure.Unauthorized, SheetsFailure.Forbidden, SheetsFailure.Forbidden, SheetsFailure.Proxy, SheetsFailure.Timeout, SheetsFailure.Http },
                new[] { 401, 403, 429, 407, 408, 500 }.Select(GoogleAuth.Classify).ToArray());
            SignIn();
            // Caches an access token from the first server.
            Access();
            using var other = new Server();               // a service that issued neither token
            Environment.SetEnvironmentVariable("ANTLION_GOOGLE_HOST", other.BaseUrl);
            // The second server rejects the cached token, giving Unauthorized.
            var e = Fails(() => Wait(_backend.CreateWorkbookAsync("Stadium", new[] { "00_README" }, null, CancellationToken.None)));
            Assert.Equal(SheetsFailure.Unauthorized, e.Kind);
            // The 401 dropped the cached access, so Access tries to refresh against the second
            // server. That server never issued the token, which gives NeedsSignIn instead of the
            // cached token coming back.
            Assert.Equal(SheetsFailure.NeedsSignIn, Fails(() => Access()).Kind);   // refreshed where it was never issued
        }
    }
}
