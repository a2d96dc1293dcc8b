/*
 * Exercises the read-only archive API with signed-in clients against one shared WebTestServer. It
 * covers folder trees, paged message lists, search filters and sort order, message details, body,
 * attachments, EML download and the static GUI files. The admin sees every folder, while bob is
 * limited to Inbox and its subfolder. For bob, anything outside those folders answers 404 with the
 * same text as an unknown route.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MailVault.Core.Localization;
using MailVault.Web;
using static MailVault.Tests.Web.WebTestServer;

namespace MailVault.Tests.Web;

/// <summary>Reading jobs, all against one started server.</summary>
public class WebArchiveTests(WebTestServer t) : IClassFixture<WebTestServer>
{
    [Fact]
    public async Task Folders_and_messages_for_admin_and_limited_user()
    {
        using var admin = await t.SignedIn("admin");
        var roots = await Json(await admin.GetAsync("/api/folders"));
        Assert.Equal(["Inbox", "Private"], roots.EnumerateArray().Select(f => f.GetProperty("name").GetString()));
        // The recursive listing includes Sub, so Inbox has 2 messages in total. With limit 1 the
        // newer Html mail comes first, and offset 1 returns the March mail.
        var inbox = await Json(await admin.GetAsync($"/api/folders/{t.Inbox}/messages?recursive=true&limit=1"));
        Assert.Equal(2, inbox.GetProperty("total").GetInt64());
        Assert.Equal([t.Html], Ids(inbox));
        Assert.Equal([t.Plain], Ids(await Json(await admin.GetAsync($"/api/folders/{t.Inbox}/messages?recursive=true&offset=1"))));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/folders/999/messages")).StatusCode);

        using var bob = await t.SignedIn("bob");
        // Bob's tree has only Inbox at the root, with Sub as its child; Private does not appear.
        var only = Assert.Single((await Json(await bob.GetAsync("/api/folders"))).EnumerateArray());
        Assert.Equal("Inbox", only.GetProperty("path").GetString());
        Assert.Equal("Sub", only.GetProperty("children")[0].GetProperty("name").GetString());
        Assert.Equal([t.Html], Ids(await Json(await bob.GetAsync($"/api/folders/{t.Sub}/messages"))));
        (await bob.GetAsync($"/api/messages/{t.Html}")).EnsureSuccessStatusCode();
        // Each path reaches Private or its message, plus one unknown route. All of them give the
        // same not-found text, so a limited user cannot tell a folder he may not read from one
        // that does not exist.
        foreach (var path in new[] { $"/api/folders/{t.Private}/messages", $"/api/messages/{t.Secret}", $"/api/messages/{t.Secret}/body",
                     $"/api/messages/{t.Secret}/eml", $"/api/messages/{t.Secret}/attachments/0", $"/api/search?folder={t.Private}", "/api/nothing" })
            Assert.Equal(CoreText.T("Web_NotFound"), await Error(await bob.GetAsync(path), HttpStatusCode.NotFound));
        // Bob's search is confined to his folders, so Secret, which also matches "invoice", is
        // left out.
        Assert.Equal([t.Plain], Ids(await Json(await bob.GetAsync("/api/search?q=invoice"))));
    }

    /// <summary>
    /// Expected names are listed in result order, with "+" added when hasMore is set. The default
    /// order puts the May mail Secret before the March mail Plain, and relevance sort gives the
    /// reverse here. has:yes matches only the mail with an attachment. An empty query returns
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData("q=invoice", "Secret,Plain")]
    [InlineData("q=invoice&attachments=no&sort=relevance", "Plain,Secret")]
    [InlineData("q=from:alice", "Plain")]
    [InlineData("q=has:yes", "Html")]
    [InlineData("q=year:2024 invoice", "Secret,Plain")]
    [InlineData("range=30d", "Html")]
    [InlineData("dateFrom=2024-04-01&dateTo=2024-12-31", "Secret")]
    [InlineData("q=invoice&limit=1", "Secret+")]
    [InlineData("q=invoice&limit=1&offset=1", "Plain")]
    [InlineData("folder={Inbox}", "Html,Plain")]
    [InlineData("", "")]
    public async Task Search(string query, string expected)
    {
        using var c = await t.SignedIn("admin");
        var names = new Dictionary<long, string> { [t.Plain] = "Plain", [t.Html] = "Html", [t.Secret] = "Secret" };
        // "{Inbox}" is replaced with the real folder id, which exists only once the fixture has
        // stored the folder.
        var page = await Json(await c.GetAsync("/api/search?" + query.Replace("{Inbox}", t.Inbox.ToString())));
        var found = string.Join(",", Ids(page).Select(id => names[id])) + (page.GetProperty("hasMore").GetBoolean() ? "+" : "");
        Assert.Equal(expected, found);
    }

    [Fact]
    public async Task Bad_search_gives_400_with_its_message()
    {
        using var c = await t.SignedIn("admin");
        // Each invalid parameter gives 400 with its own localised message; errors in the query
        // language quote the faulty token.
        foreach (var (query, error) in new[]
                 {
                     ("q=year:abc", CoreText.F("Search_BadYear", "year:abc")),
                     ("q=before:someday", CoreText.F("Search_BadDate", "before:someday")),
                     ("dateFrom=2024-02-30", CoreText.T("Web_BadDate")),
                     ("range=forever", CoreText.T("Web_BadRange")),
                     ("sort=size", CoreText.T("Web_BadSort")),
                     ("folder=x", CoreText.T("Web_BadFolder")),
                 })
            Assert.Equal(error, await Error(await c.GetAsync("/api/search?" + query), HttpStatusCode.BadRequest));
    }

    [Fact]
    public async Task Message_body_attachment_and_eml()
    {
        using var c = await t.SignedIn("bob");
        var m = await Json(await c.GetAsync($"/api/messages/{t.Html}"));
        Assert.Equal("Photos", m.GetProperty("subject").GetString());
        Assert.Equal("Inbox/Sub", m.GetProperty("folderPath").GetString());
        Assert.True(m.GetProperty("hasHtml").GetBoolean());
        var att = m.GetProperty("attachments").EnumerateArray().Single(a => a.GetProperty("name").GetString() == "report.pdf");

        var body = await c.GetAsync($"/api/messages/{t.Html}/body");
        var html = await body.Content.ReadAsStringAsync();
        Assert.Equal("text/html", body.Content.Headers.ContentType!.MediaType);
        // The script is removed and the cid: image is inlined as a data URI from the linked
        // resource. The policy header starts with a sandbox and allows no http source.
        Assert.DoesNotContain("<script", html, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("<img src=\"data:image/png;base64,iVBORw==\">", html);
        Assert.StartsWith("sandbox", body.Headers.GetValues("Content-Security-Policy").Single());
        Assert.DoesNotContain("http", body.Headers.GetValues("Content-Security-Policy").Single());
        // a link in plain text takes the whole address, "&" too
        Assert.Contains("<a href=\"https://example.com/pay?a=1&amp;b=2\"", await c.GetStringAsync($"/api/messages/{t.Plain}/body"));

        var file = await c.GetAsync($"/api/messages/{t.Html}/attachments/{att.GetProperty("index").GetInt32()}");
        Assert.Equal(Pdf, await file.Content.ReadAsByteArrayAsync());
        Assert.Equal("report.pdf", file.Content.Headers.ContentDisposition!.FileName);
        // Index 9 lies past the end of the attachment list, so the request gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/api/messages/{t.Html}/attachments/9")).StatusCode);

        var eml = await c.GetAsync($"/api/messages/{t.Html}/eml");
        // The EML download returns exactly the stored raw bytes, and the file is named after the
        // subject.
        Assert.Equal(t.HtmlRaw, await eml.Content.ReadAsByteArrayAsync());
        Assert.Equal("Photos.eml", eml.Content.Headers.ContentDisposition!.FileName);
    }

    [Theory]
    [InlineData("/", "text/html", "/app.js")]
    [InlineData("/index.html", "text/html", "/app.css")]
    [InlineData("/app.js", "text/javascript", "X-MailVault")]
    [InlineData("/app.css", "text/css", "body")]
    public async Task Gui_files_are_served_with_their_types(string path, string type, string content)
    {
        // The client is not signed in, so the GUI files are served to anonymous clients, each with
        // a policy that limits scripts to the server's own origin.
        using var c = t.Client();
        var r = await c.GetAsync(path);
        Assert.Equal(type, r.Content.Headers.ContentType!.MediaType);
        Assert.Contains(content, await r.Content.ReadAsStringAsync());
        Assert.Contains("script-src 'self'", r.Headers.GetValues("Content-Security-Policy").Single());
    }
}
