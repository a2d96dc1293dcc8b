/*
 * Covers sign-in, session and request-guard rules of the web server through the shared helpers
 * Post, Login, Json and Error. Sessions are expected to end as soon as the stored user is
 * disabled, given a new password or deleted. Five failed logins lock the account even for the
 * right password. Every POST needs the X-MailVault header and, when an Origin is sent, the
 * server's own origin.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MailVault.Core.Localization;
using MailVault.Web;
using static MailVault.Tests.Web.WebTestServer;

namespace MailVault.Tests.Web;

/// <summary>Sign-in jobs; each test changes users or the throttle, so each has its own server.</summary>
public class WebSignInTests
{
    [Fact]
    public async Task Login_me_and_logout()
    {
        await using var t = await WebTestServer.StartAsync();
        using var c = t.Client();
        Assert.Equal(CoreText.T("Web_NotSignedIn"), await Error(await c.GetAsync("/api/me"), HttpStatusCode.Unauthorized));
        Assert.Equal(CoreText.T("Web_LoginFailed"), await Error(await Login(c, "admin", "wrong password"), HttpStatusCode.Unauthorized));
        // User names match regardless of case: "ADMIN" signs in and the reply names "admin".
        Assert.Equal("admin", (await Json(await Login(c, "ADMIN"))).GetProperty("user").GetString());
        var me = await Json(await c.GetAsync("/api/me"));
        Assert.True(me.GetProperty("isAdmin").GetBoolean());
        Assert.NotNull(t.Users.Find("admin")!.LastLoginUtc);
        Assert.Equal(HttpStatusCode.NoContent, (await c.SendAsync(Post("/api/logout"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/api/me")).StatusCode);
    }

    [Fact]
    public async Task Repeated_failures_lock_out_even_the_right_password()
    {
        await using var t = await WebTestServer.StartAsync();
        using var c = t.Client();
        // Five wrong passwords in a row for bob; the sixth attempt, with the right password, gets
        // 429 and a positive Retry-After.
        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await Login(c, "bob", "wrong password")).StatusCode);
        var r = await Login(c, "bob");
        Assert.Equal(HttpStatusCode.TooManyRequests, r.StatusCode);
        Assert.True(r.Headers.RetryAfter?.Delta > TimeSpan.Zero);
    }

    [Fact]
    public async Task Disabled_changed_or_deleted_user_is_signed_out()
    {
        await using var t = await WebTestServer.StartAsync();
        using var c = await t.SignedIn("bob");
        var bob = t.Users.Find("bob")!.Clone();
        bob.Enabled = false;
        // Disabling ends the open session at once and blocks new logins. Upsert with a null
        // password keeps the old one, as the later login with the default password shows.
        t.Users.Upsert(bob, null);
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/api/me")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login(c, "bob")).StatusCode);

        bob.Enabled = true;
        t.Users.Upsert(bob, null);
        (await Login(c, "bob")).EnsureSuccessStatusCode();
        // Saving the user with a new password ends the session as well; deleting the user does the
        // same further down.
        t.Users.Upsert(bob.Clone(), "another password");
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/api/me")).StatusCode);

        (await Login(c, "bob", "another password")).EnsureSuccessStatusCode();
        t.Users.Delete("bob");
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/api/me")).StatusCode);
    }

    [Fact]
    public async Task Posts_need_the_header_and_the_own_origin()
    {
        await using var t = await WebTestServer.StartAsync();
        using var c = t.Client();
        // Built by hand so that it lacks the X-MailVault header that Post adds.
        var noHeader = new HttpRequestMessage(HttpMethod.Post, "/api/login") { Content = JsonContent.Create(new { user = "admin", password = Password }) };
        Assert.Equal(CoreText.T("Web_Forbidden"), await Error(await c.SendAsync(noHeader), HttpStatusCode.Forbidden));
        // A foreign Origin header is refused, while the server's own origin passes.
        foreach (var (origin, status) in new[] { ("http://evil.example", HttpStatusCode.Forbidden), (t.Origin, HttpStatusCode.OK) })
        {
            var req = Post("/api/login", new { user = "admin", password = Password });
            req.Headers.Add("Origin", origin);
            Assert.Equal(status, (await c.SendAsync(req)).StatusCode);
        }
        // PostAsync also sends no X-MailVault header, so even logout is forbidden. A JSON string
        // in place of an object gives 400.
        Assert.Equal(HttpStatusCode.Forbidden, (await c.PostAsync("/api/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.SendAsync(Post("/api/login", "no object"))).StatusCode);
    }
}
