/*
 * Builds a small archive and user store in a temp folder and starts WebArchiveServer on it. It
 * serves either as an xUnit class fixture or, through StartAsync, as a server owned by one test.
 * The constructor fills in folders, messages and users. InitializeAsync must run before Origin,
 * Client or SignedIn are used, because Server is null until then. The static helpers build guarded
 * POSTs, log in, and read JSON bodies or error texts while asserting the status. DisposeAsync
 * stops the server before closing the archive and deleting the folder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MailVault.Core;
using MailVault.Web;
using MimeKit;

namespace MailVault.Tests.Web;

/// <summary>A started web server over a small archive: Inbox (Plain) with Sub (Html), Private (Secret);
/// users "admin" and "bob" (Inbox only), both with the password <see cref="Password"/>. Also a class fixture.</summary>
public sealed class WebTestServer : IAsyncLifetime, IAsyncDisposable
{
    public const string Password = "correct horse";
    /// <summary>
    /// Attachment content that the attachment download is compared against byte for byte.
    /// </summary>
    public static readonly byte[] Pdf = [37, 80, 68, 70, 1, 2, 3];
    private readonly TempDir _dir = new();
    public MailArchive Archive { get; }
    public WebUserStore Users { get; }
    public WebArchiveServer Server { get; private set; } = null!;
    /// <summary>
    /// Ids returned by the archive, used by tests to build URLs and to map results back to names.
    /// </summary>
    public long Inbox, Sub, Private, Plain, Html, Secret;
    public byte[] HtmlRaw = [];

    public WebTestServer()
    {
        Archive = MailArchive.Open(_dir.Path);
        Inbox = Archive.EnsureFolderPath(["Inbox"]);
        Sub = Archive.EnsureFolderPath(["Inbox", "Sub"]);
        Private = Archive.EnsureFolderPath(["Private"]);
        Plain = Store(Inbox, Mail("Alice <alice@example.com>", "Invoice March", new DateTime(2024, 3, 1), new TextPart("plain") { Text = "Please pay the invoice: https://example.com/pay?a=1&b=2" }));
        var b = new BodyBuilder { HtmlBody = "<p>Hi<script>alert(1)</script><img src=\"cid:logo\"></p>" };
        b.LinkedResources.Add("logo.png", new byte[] { 137, 80, 78, 71 }).ContentId = "logo";
        b.Attachments.Add("report.pdf", Pdf);
        // Dated two days before now, so it alone falls inside a 30-day range. Its raw bytes are
        // kept to compare with the EML download.
        HtmlRaw = Raw(Mail("Carol <carol@example.com>", "Photos", DateTime.Now.AddDays(-2), b.ToMessageBody()));
        // The result is unwrapped directly, so a null from StoreMessage makes the fixture throw
        // here.
        Html = Archive.StoreMessage(Sub, HtmlRaw)!.Value;
        Secret = Store(Private, Mail("Dave <dave@example.com>", "Salary invoice", new DateTime(2024, 5, 1), new TextPart("plain") { Text = "Confidential." }));
        Users = new WebUserStore(_dir.Path);
        Users.Upsert(new WebUser { UserName = "admin", IsAdmin = true }, Password);
        // Bob is granted only Inbox; the archive tests show that its subfolder Sub is readable
        // through that grant.
        Users.Upsert(new WebUser { UserName = "bob", AllowedFolderIds = [Inbox] }, Password);
    }

    /// <summary>
    /// Port 0 lets the server choose a free port, which Origin later reads back from Server.Port.
    /// </summary>
    public async Task InitializeAsync()
        => Server = await WebArchiveServer.StartAsync(Archive, Users, new WebServerOptions { Port = 0, LanAccess = false });

    public static async Task<WebTestServer> StartAsync()
    {
        var t = new WebTestServer();
        await t.InitializeAsync();
        return t;
    }

    private static MimeMessage Mail(string from, string subject, DateTime date, MimeEntity body)
    {
        var m = new MimeMessage { Subject = subject, Date = date, Body = body };
        m.From.Add(MailboxAddress.Parse(from));
        m.To.Add(MailboxAddress.Parse("me@example.com"));
        return m;
    }

    private static byte[] Raw(MimeMessage m)
    {
        using var ms = new MemoryStream();
        m.WriteTo(ms);
        return ms.ToArray();
    }

    private long Store(long folder, MimeMessage m) => Archive.StoreMessage(folder, Raw(m))!.Value;

    public string Origin => $"http://127.0.0.1:{Server.Port}";

    public HttpClient Client() => new() { BaseAddress = new Uri(Origin) };

    public static HttpRequestMessage Post(string path, object? body = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = body is null ? null : JsonContent.Create(body) };
        // The server requires this header on every POST; without it a request gets 403.
        req.Headers.Add("X-MailVault", "1");
        return req;
    }

    public static Task<HttpResponseMessage> Login(HttpClient c, string user, string password = Password)
        => c.SendAsync(Post("/api/login", new { user, password }));

    public static async Task<JsonElement> Json(HttpResponseMessage r)
    {
        // On failure the assert message shows the status code and the body text, so the reason for
        // a rejected request is visible.
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {await r.Content.ReadAsStringAsync()}");
        return await r.Content.ReadFromJsonAsync<JsonElement>();
    }

    public static async Task<string> Error(HttpResponseMessage r, HttpStatusCode status)
    {
        Assert.Equal(status, r.StatusCode);
        // Error replies carry their text in an "error" property, which is what the sign-in and
        // search tests compare.
        return (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString()!;
    }

    public static List<long> Ids(JsonElement page) => page.GetProperty("messages").EnumerateArray().Select(m => m.GetProperty("id").GetInt64()).ToList();

    public async Task<HttpClient> SignedIn(string user)
    {
        var c = Client();
        (await Login(c, user)).EnsureSuccessStatusCode();
        return c;
    }

    /// <summary>
    /// Both dispose interfaces lead to the same teardown, so the fixture lifetime and "await using"
    /// behave alike.
    /// </summary>
    ValueTask IAsyncDisposable.DisposeAsync() => new(DisposeAsync());

    public async Task DisposeAsync()
    {
        // The server is stopped first, then the archive is closed; the folder is deleted last,
        // once nothing holds its files.
        await Server.DisposeAsync();
        Archive.Dispose();
        _dir.Dispose();
    }
}
